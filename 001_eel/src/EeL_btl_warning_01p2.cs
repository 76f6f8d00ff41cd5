/*
 * Drives a short warning sprite. While the plug is enabled and the base allows emission, upd_001
 * counts m_emit_frame down in 10-frame steps and claims a free slot, but only while m_emit_count
 * is below 1. upd_002 then ages every live particle, retires it after 110 frames and writes its
 * quad, colors and UVs. During the first tenth of its life the quad spins to -180 degrees, shrinks
 * from four times to normal size and fades in, while its brightness pulses on a 20-frame cycle.
 * Update pushes both vertices and UVs to the mesh because the UVs are rotated every frame.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_warning_01p2 : rhyme.rymFXParticle2Base
	{
		// -----------------------------------------------
		public EeL_btl_warning_01p2() : base(3) {}
		// -----------------------------------------------
		private class Ptcl
		{
			public Vector3 pos; // パーティクルのローカル座標
			public Vector3 init_pos;
			/// <summary>
			/// float.MaxValue marks a free slot; any other value is the live particle's age in
			/// frames.
			/// </summary>
			public float  frame = float.MaxValue; // パーティクルの年齢
		}

		// -----------------------------------------------
		private class Block
		{
			// !! number of ptcl must be power of 2 !!
			public int use_count; // エミッタが使っている数
			public int idx_top;   // 頂点トップのインデックス
			/// <summary>
			/// Slot i of a block drives vertices idx_top + i*4 to idx_top + i*4 + 3.
			/// </summary>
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
		/// <summary>
		/// A single block, so the slot search and the update loop only ever see block 0.
		/// </summary>
		private Block[] m_blocks = new Block[1];

		// -----------------------------------------------
		/**
		 * 初期化処理。
		 */
		public override void Init()
		{
			m_max_ptcl_num    = 11;
			Vector2[] vec2 = new Vector2[] {
				new Vector2(0, 0),
				new Vector2(0, 0),
				new Vector2(0, 0),
				new Vector2(0, 0),
			};
			// The 16 passed here matches the 16 slots of the one block; the all-zero corner UVs
			// are overwritten for live particles by SetVtxUVRot in upd_002.
			this.InitMesh(16,
				new Color(1,1,1,1) * m_plug.real_color,
				vec2);

			for ( int i = 0; i < 1; i++ )
			{
				// i*64 gives each block its own 64-vertex range, which is 16 particles times 4
				// corners.
				m_blocks[i] = new Block(i * 64);
			}
		}
		public override void Update( Camera camera, float elapsed_frame )
		{
			this.upd_001(elapsed_frame, m_fx.GetCurFrame(), true);
			m_mesh.vertices	= m_verts;
			m_mesh.uv		= m_uvs;
		}

		private void upd_001( float elapsed_frame, float cur_frame, bool enable_skip )
		{
			float now = cur_frame - m_plug.start;
			bool is_emit = m_plug.IsEnable(cur_frame);

			if ( is_emit && this.CanEmit() )
			{
				// Overshoot is kept: if the timer falls from 2 to -3, the loop below emits with ot
				// = 3 and then adds 10, leaving 7 frames until the next emission.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 )
				{
					Vector3 init_pos = m_plug.transform.position;
					// ローカル座標にした場合でも、発生時は親座標で生成
					for ( ; m_emit_frame<=0 ; m_emit_frame+=10 )
					{
						float t  = now;
						float et = t/m_plug.frame_num;
						float ot = -m_emit_frame;
						// An emission that is older than the 110-frame lifetime would already be
						// dead, so it is skipped, but the timer still advances by 10.
						if ( ot > 110f ) // 10f*11
						{
							continue;
						}
						// Once m_emit_count reaches 1, nothing more is emitted here.
						if (!(m_emit_count < 1))
						{
							continue;
						}

						m_emit_count++;

						// エミット位置のパーティクルを取得
						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// The first pass scans from the saved cursor to slot 15, and the second
						// pass scans again from slot 0. Setting a to 0 ends the outer loop after a
						// hit.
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
						// find_x was reset to 0 after the last pass and find_y wrapped to 0, so
						// slot 0 of block 0 is stored as the next start.
						m_find_x = find_x;
						m_find_y = find_y;

						// All 16 slots are live, so this emission is dropped.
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

			// This runs even while emission is off, so live particles still age out.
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
			// With zero elapsed time, particles are redrawn without aging or retiring.
			bool update_anim = elapsed_frame > 0f;

			Vector2 uv1 = new Vector2(0, 0);
			Vector2 uv2 = new Vector2(1, 1);
			Vector2 px;
			Vector2 py;
			Color col = m_plug.real_color;
			Color c;
			m_update_color = true;

			
			Quaternion rot;
			Vector3 scale = new Vector3(1, 1, 1);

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

				// This is a local countdown of live particles still to visit, so the slot loop can
				// stop after the last one.
				int use_count = blk.use_count;

				{ // アニメ＆ビルボード行列計算
				for ( int i=15; i>=0 ; i-- )
				{
					Ptcl ptcl = blk.ptcls[i];

					// 有効なパーティクルのみ処理
					if ( ptcl.frame == float.MaxValue )
					{
						continue;
					}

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

							// Past 110 frames the quad is cleared, the slot is freed for upd_001,
							// and both counters drop.
							if ( ptcl.frame > 110 ) // 10 * 11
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
								// et runs from 0 to 1 over 110 frames; for example, frame 5.5
								// gives 0.05.
								et = val/110f;
							}

						}
						else
						{
							float val = ptcl.frame;
							et = val/110f;
						}
					}

					float rad; // 回転についての処理
					{
						float et_inner = et;

						// The intro is the first 10% of life, or 11 frames: et 0.05 becomes 0.5
						// and gives -90 degrees. After the intro the angle holds at -180.
						if ( et_inner < 0.1000000f )
						{
							et_inner *= 10;
							rad = /* -180 */ -180.000000f * et_inner * rhyme.rymUtil.F_DEG_TO_RAD;


						}
						else
						{
							et_inner = (et_inner - 0.1000000f) * 1.111111f;
							rad = /* -180 */ -180.000000f * rhyme.rymUtil.F_DEG_TO_RAD;


						}
					}
					rhyme.rymUtil.QuaternionZXY( out rot, rad, 0, 0);

					{ // スケール処理
						float vx;
						{
							float et_inner = et;
							if ( et_inner < 0.1000000f )
							{
								et_inner *= 10;
	

								// During the intro the scale goes from 4 to 1: at et 0.05, 4 -
								// 3*0.5 = 2.5, so scale.x is 625 and scale.y is 156.25.
								vx = 4f + ( -3f)*et_inner;

							}
							else
							{
								et_inner = (et_inner - 0.1000000f) * 1.111111f;

								vx = 1;
							}
						}

						float vy;
						{
							float et_inner = et;
							if ( et_inner < 0.1000000f )
							{
								et_inner *= 10;
	

								vy = 4f + ( -3f)*et_inner;

							}
							else
							{
								et_inner = (et_inner - 0.1000000f) * 1.111111f;

								vy = 1;
							}
						}

						scale.x = 250.000000f * vx;
						scale.y = 62.5000000f * vy;
					}
					{ // カラー処理

						float r;
						float g;
						float b;
						{
							float ot_inner = ptcl.frame;
							float func;
							// Brightness is a triangle wave on the fractional part of frame/20.
							// Frame 0 gives 1, frame 5 gives 0.5, frame 10 gives 0, and frame 15
							// gives 0.5 again.
							func = ot_inner * 0.0500000f;
							if(func > 1f)
							{
								func = func - (int)func;
							}
							if(func < 0.5000000f)
							{
								func *= 2;
								r = 1f - func;
								g = 1f - func;
								b = 1f - func;
							}
							else
							{
								func = (func - 0.5000000f) * 2;
								r = func;
								g = func;
								b = func;
							}
	
						}
						c.r = col.r * r;
						c.g = col.g * g;
						c.b = col.b * b;
						
						
						float a;
						{
							float et_inner = et;
							// Alpha rises linearly over the same 11-frame intro and then stays at
							// full plug alpha.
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
					{ // UV アニメーション・バッファへの格納
						px.x = uv1.x;
						py.x = uv2.x;
						px.y = uv1.y;
						py.y = uv2.y;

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
						// rot is combined with the transform rotation qt before Rot2Vec derives
						// the quad's edge vectors from it.
						rhyme.rymUtil.QuaternionMul(ref rot, ref qt);
						pos.x	+= trans.x;
						pos.y	+= trans.y;
						pos.z	+= trans.z;
						this.Rot2Vec(out vec_x, out vec_y, ref rot);
						pos.x	-= trans.x;
						pos.y	-= trans.y;
						pos.z	-= trans.z;

						float scl_x	= scale.x * scl.x;
						float scl_y	= scale.y * scl.y;
						vec_x.x		*= scl_x;
						vec_x.y		*= scl_x;
						vec_x.z		*= scl_x;

						vec_y.x		*= scl_y;
						vec_y.y		*= scl_y;
						vec_y.z		*= scl_y;

						this.SetVtxPos( idx, ref pos, ref vec_x, ref vec_y );
						{
							float rad_inner;
							{
								float et_inner = et;
								// The UV angle reaches 180 degrees with the intro and is passed
								// negated, so the texture turns in the same direction as the quad.
								if ( et_inner < 0.1000000f )
								{
									et_inner *= 10;
		

									rad_inner = /* 180 */ 180.000000f * et_inner * rhyme.rymUtil.F_DEG_TO_RAD;

								}
								else
								{
									et_inner = (et_inner - 0.1000000f) * 1.111111f;

									rad_inner = /* 180 */ 180.000000f * rhyme.rymUtil.F_DEG_TO_RAD;

								}
							}
							rymFXParticle2Base.SetVtxUVRot( uvv_arr, idx, -rad_inner, ref px, ref py);
						}

						rymFXParticle2Base.SetVtxColor(  cc_arr, idx, ref c);

						// This stops once every particle counted at block start has been drawn or
						// retired.
						if((use_count=use_count-1) == 0)
						{
							break;
						}
					}
				}}
			}
		}
		// -----------------------------------------------
	}
}
