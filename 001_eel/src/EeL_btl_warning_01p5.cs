/*
 * Shows one spinning quad. upd_001 runs a 120-frame emission timer but emits only while
 * m_emit_count is below 1, and upd_002 ages the particle, retires it after 120 frames and writes
 * its vertices. The quad turns 720 degrees over its life at 32 by 32 times the transform scale and
 * keeps the plug color unchanged. Colors are written only when the plug or this object flags an
 * update, and Update pushes only the vertex array.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	internal class EeL_btl_warning_01p5 : rhyme.rymFXParticle2Base
	{
		// -----------------------------------------------
		public EeL_btl_warning_01p5() : base(10) {}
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
		/// <summary>
		/// This is one block of 16 slots, driving vertices 0 to 63.
		/// </summary>
		private Block[] m_blocks = new Block[1];

		// -----------------------------------------------
		/**
		 * 初期化処理。
		 */
		public override void Init()
		{
			m_max_ptcl_num    = 1;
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
				// The timer steps by 120 frames; an overshoot above 120 is skipped as already
				// expired.
				m_emit_frame -= elapsed_frame;
				if ( m_emit_frame <= 0 )
				{
					Vector3 init_pos = m_plug.transform.position;
					// ローカル座標にした場合でも、発生時は親座標で生成
					for ( ; m_emit_frame<=0 ; m_emit_frame+=120 )
					{
						float t  = now;
						float et = t/m_plug.frame_num;
						float ot = -m_emit_frame;
						if ( ot > 120f )
						{
							continue;
						}
						// Once m_emit_count reaches 1, no further particle is emitted here.
						if (!(m_emit_count < 1))
						{
							continue;
						}

						m_emit_count++;

						// エミット位置のパーティクルを取得
						Ptcl ptcl = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// The search scans from the saved cursor to slot 15, then once more from
						// slot 0.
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

						// When every slot is live, this emission is dropped.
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

			// This copies the plug color, which is written unchanged to each live quad.
			Color col = new Color(m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a);
			// Vertex colors are rewritten only when the plug or this object flags a color change.
			bool update_color = m_plug.update_color || m_update_color;
			
			Quaternion rot;
			// The 32 by 32 size is multiplied by the transform scale once here, since it is the
			// same for every particle.
			Vector3 scale = new Vector3(32, 32, 1);
			{
				scale.x = scale.x * scl.x;
				scale.y = scale.y * scl.y;
				scale.z = scale.z * scl.z;
			}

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

					// Slot i drives four vertices starting at idx_top + i*4.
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

							// After 120 frames the quad is cleared and the slot is freed.
							if ( ptcl.frame > 120 )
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
								et = val/120f;
							}

						}
						else
						{
							float val = ptcl.frame;
							et = val/120f;
						}
					}

					{ // 回転計算

						float func;
						func = et;
						float rot_z;
						// The quad makes two full turns over its life: et 0.25 gives 180 degrees
						// and et 0.5 gives 360.
						rot_z = func * 720;
						rhyme.rymUtil.QuaternionZXY( out rot, 0, 0, rot_z * rhyme.rymUtil.F_DEG_TO_RAD);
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
					pos.x	+= trans.x;
					pos.y	+= trans.y;
					pos.z	+= trans.z;
					// Rot2VecBB turns the spin into the quad's edge vectors, which are then sized
					// by scale.
					this.Rot2VecBB( out vec_x, out vec_y, ref rot);
					pos.x	-= trans.x;
					pos.y	-= trans.y;
					pos.z	-= trans.z;

					vec_x.x		*= scale.x;
					vec_x.y		*= scale.x;
					vec_x.z		*= scale.x;
					vec_y.x		*= scale.y;
					vec_y.y		*= scale.y;
					vec_y.z		*= scale.y;
					this.SetVtxPos( idx, ref pos, ref vec_x, ref vec_y );
					if(update_color)
					{ // カラー処理
						rymFXParticle2Base.SetVtxColor(  cc_arr, idx, ref col);

					}
					// This stops after the last live particle counted for this block.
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
