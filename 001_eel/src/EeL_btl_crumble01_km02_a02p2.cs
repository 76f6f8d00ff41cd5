/*
 * Emits and animates pooled billboard quads for one part of a particle effect. Init tints the mesh
 * and builds two blocks of 16 particle slots, each block owning a run of 4 vertices per slot. Each
 * Update, updateMain emits up to two particles per 2-frame interval while the plug is enabled and
 * CanEmit allows it, taking free slots from a round-robin cursor (m_find_x, m_find_y). MainStep
 * then ages, moves and retires every live slot and writes its vertices, UVs and colors, and Update
 * pushes vertices and UVs to the mesh. A slot whose frame is float.MaxValue is free; emission,
 * MainStep and Ptcl all rely on that sentinel.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	// EeL_btl_crumble01_km02_a02 : 石片飛び散る系
	// Parts2:地面から弾ける石
	internal class EeL_btl_crumble01_km02_a02p2 : rymFXParticle2Base
	{
		#region インスタンス
		// コンストラクタ
		public EeL_btl_crumble01_km02_a02p2() : base(2) {}
		#endregion

		#region 初期化
		// 初期化
		public override void Init()
		{
			// 最大パーティクル数
			m_max_ptcl_num = 30;
			// UVアニメーション用座標計算
			Vector2[] uvs = new Vector2[4]{
				new Vector2(0.00f, 0.00f),
				new Vector2(0.00f, 0.00f),
				new Vector2(0.00f, 0.00f),
				new Vector2(0.00f, 0.00f),
			};
			// パーティクル初期化
			InitMesh(	32, m_plug.real_color * new Color(0.502935f, 0.502935f, 0.491194f, 1.0f), uvs);	// 最大頂点数,色,uv
			// 頂点ブロック初期化
			for(int i = 0;i < 2;i++) {
				// idx_top is the block's first vertex index: block 0 starts at 0 and block 1 at
				// 16*4 = 64, matching the idx_top + i*4 used in MainStep.
				m_blocks[i] = new Block( i*Block.MAX_PTCL*4 );
			}
		}
		#endregion

		#region アップデート
		// アップデート(メインスレッド)
		public override void Update(Camera camera, float elapsed_frame)
		{
			updateMain(elapsed_frame, m_fx.GetCurFrame(), true);// elapsed_frame, cur_frame, スキップチェック有効
			
			// メッシュ更新
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
		}

		// アップデート(メインスレッド)
		private void updateMain(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable(cur_frame);

			if( is_enable && CanEmit() )
			{
				// パーティクルの発生
				m_emit_frame -= elapsed_frame;
				// m_emit_frame counts down by the elapsed frames, and the loop below emits one
				// batch per 2-frame interval that has passed. Example: 0.5 with 5 elapsed frames
				// gives -4.5, so batches run at -4.5, -2.5 and -0.5 and the counter stops at 1.5.
				if(m_emit_frame <= 0)
				{
					// 最初から最後まで等間隔でパーティクルが出るように計算
					Vector3 translate = m_plug.transform.position;

					while(m_emit_frame <= 0)
					{
						float start_frame = frame;
						float ptcl_ratio = start_frame / m_plug.frame_num;

						for(int j = 2; j > 0; j--) {
							// パーティクルの寿命
							float ptcl_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);

							// A negative m_emit_frame backdates the particle; one backdated past
							// its whole life would already be dead, so it is skipped.
							if(m_emit_frame < -ptcl_life) {
								continue;
							}

							// パーティクルの設定
							Ptcl ptcl = null;
							// The search starts at the saved cursor, and i counts the slots
							// visited (32 in total), so a full pool ends after one pass with ptcl
							// still null.
							int find_x = m_find_x;
							int find_y = m_find_y;
							for(int i = 2 * Block.MAX_PTCL; i > 0; )
							{
								Block block = m_blocks[ find_y ];
								//x < MAX_PTCLはif文>forでもOKだが、インテルは条件にif文を使う癖があるので、forにしておく
								for(; find_x < Block.MAX_PTCL; find_x++, i--)
								{
									if(block.ptcls[ find_x ].frame == float.MaxValue) {	// frameに開始前の値が入っていれば、パーティクル空きあり
										ptcl = block.ptcls[ find_x ];
										block.use_count++;	// 使用数+
										m_active_num++;	// 総使用数+
										m_find_x = find_x + 1;	// 次回検索するパーティクル位置をバックアップ
										m_find_y = find_y;
										i = 0;				// 空きありで終了
										break;
									}
								}
								find_x = 0;
								if(++find_y >= 2) { find_y = 0; }
							}
							// The outer loop resets find_x and advances find_y even after a hit,
							// so this stores slot 0 of the block after the last one searched
							// (wrapping to block 0), replacing the values set at the hit.
							m_find_x = find_x;
							m_find_y = find_y;
							
							if(ptcl == null) { continue; }

							// 発生位置に配置
							ptcl.life = ptcl_life;
							// On its first MainStep the particle's frame becomes the positive
							// backdate and it moves by that amount, so particles from one catch-up
							// batch stay evenly spaced.
							ptcl.frame = m_emit_frame;		// 発生した時間分マイナスさせているのは、ずれを考慮

							// 座標
							ptcl.init_pos = translate;
							float sin, cos;
							rymSinCos.Get( m_rand.GetFloat(Mathf.PI), out sin, out cos );	// 楕円形に散布
							float rand_radius = m_rand.GetFloat();
							// The square root of the random radius spreads start points over the
							// ellipse's area (0.1 wide in x, 0.75 in y) rather than bunching them
							// at its centre.
							rand_radius = rymUtil.FastSqrt( rand_radius );
							ptcl.pos.x = 0.1f  * rand_radius * sin;
							ptcl.pos.y = 0.75f * rand_radius * cos;
							
							// 集中..を実現するために二乗分布
							rand_radius *= (Mathf.PI*0.5f);
							float limit_cos, limit_sin;
							rymSinCos.Get( rand_radius, out limit_sin, out limit_cos );
							rand_radius = m_rand.GetFloatSymmetry();
							if( rand_radius >= 0 ) {
								rand_radius = 1 - rand_radius*rand_radius;
							}
							else {
								rand_radius = -1 + rand_radius*rand_radius;
							}
							// limit_cos = cos(r*π/2) falls from 1 at the centre to 0 at the edge,
							// and ±(1-u²) pushes the magnitude toward 1. Example: r=0 and u=0.5
							// give z = 2*0.75*1 = 1.5, and r=1 always gives z=0.
							ptcl.pos.z = 2.0f * rand_radius * rymUtil.FastSqrt( limit_cos );

							// 回転
							float rot_z = 90.0f*rymUtil.DEG2RAD + m_rand.GetFloatSymmetry(270.0f*rymUtil.DEG2RAD);
							rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0, 0 );

							// ベクトル
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							// Direction is the start offset normalised and then jittered up to 30°
							// about each axis, so particles fly outward from the centre.
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(30.0f*rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30.0f*rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30.0f*rymUtil.DEG2RAD) );

							// スケール
							float sx, sy;
							// A single offset feeds both axes, so each quad stays square.
							float scale_base = m_rand.GetFloatSymmetry(0.25f);
							sx = 1.0f + scale_base;
							sy = 1.0f + scale_base;

							ptcl.scale_x = sx;
							ptcl.scale_y = sy;

							// 演出
							ptcl.unique = m_rand.GetUIntMax();
						}
						m_emit_frame += 2.0f;// 排出間隔
					}
				}
			}

			// MainStep runs even when nothing is emitted, so live particles keep ageing and are
			// retired.
			MainStep( elapsed_frame );	// 計算を進める
		}

		// パーティクル計算を進める
		private void MainStep(float elapsed_frame) 
		{
			Vector3 translate, scale, vtx_pos, vec_x, vec_y;
			Quaternion rotate;
			rymMatrix3x3 mtx_rot;
			bool load_trs = GetTRS(out translate, out rotate, out scale, out mtx_rot, out vtx_pos, out vec_x, out vec_y);

			// When no time has passed, particles are not moved or aged, but their vertices are
			// still rewritten from stored state.
			bool update_time = elapsed_frame > 0;	// 計算を進める

			Vector2 axis_left = new Vector2(0, 0);
			Vector2 axis_right = new Vector2(1, 1);
			Vector2 left = new Vector2();
			Vector2 right = new Vector2();
			Color c = m_plug.real_color;
			Color col = new Color( c.r * 0.502935f, c.g * 0.502935f, c.b * 0.491194f, c.a * 1.0f );
			// Because this flag is set, update_color is true and every live quad gets its full
			// color each frame.
			m_update_color = true;
			bool update_color = m_plug.update_color || m_update_color;
			Quaternion rot;
			Vector3 s = new Vector3(1,1,1);
			Vector2[] uvs = m_uvs;
			Color[] cols = m_colors;
			foreach(Block block in m_blocks)
			{
				// パーティクルが無ければ、この次のブロックにも無い
				if( block == null) { break; }
				if(block.use_count <= 0) { continue; }

				// cnt holds the live slots left in this block, so the scan stops after the last
				// one is found.
				int cnt = block.use_count;
				for(int i = Block.MAX_PTCL-1;i >= 0;i--)
				{
					Ptcl ptcl = block.ptcls[ i ];

					// パーティクルが無い
					if( ptcl.frame == float.MaxValue) { continue; }	// frameに開始前の値が入っていたら、パーティクルなし

					// 更新される
					int vtx = block.idx_top + (i*4);


					float ratio, frac, t1;
					if( update_time)
					{
						if(ptcl.frame >= 0)
						{
							frac = elapsed_frame;
							ptcl.frame += frac;
						}
						else
						{
							frac = -ptcl.frame;
							ptcl.frame = frac;
						}

						// 寿命終了
						if(ptcl.frame > ptcl.life)
						{
							// パーティクル削除
							ClearVtx(vtx);	// 座標を削除
			    			ptcl.frame = float.MaxValue;	// 開始前に設定
							block.use_count--;	// 使用数-
							m_active_num--;	// 総使用数-

							if(--cnt == 0) { break; }
							continue;
						}

						// 使用した時間と寿命から各種補間パラメータ計算
						t1 = ptcl.frame;
						ratio = t1 / ptcl.life;

						// 座標
						float ease = -ratio * (ratio - 2.0f);
						// ease = ratio*(2-ratio) rises from 0 to 1, so the per-frame step
						// 0.04*(1-ease) decays. Example: ratio 0.5 gives ease 0.75 and a step of
						// 0.01.
						frac = (0.04f + -0.04f * ease) * frac;
						ptcl.pos.x += ptcl.speed.x * frac;
						ptcl.pos.y += ptcl.speed.y * frac;
						ptcl.pos.z += ptcl.speed.z * frac;
						 
					}
					else
					{
						t1 = ptcl.frame;
						ratio = t1 / ptcl.life;
					}

					// 回転
					rot = ptcl.rot;

					// スケール
					float sx, sy;
					float sr = ratio;
					// Size drops from 1 to 0.5 over the first 10% of life and then grows back to
					// 1. Example: ratio 0.55 gives sr 0.5 and a scale of 0.75.
					if( sr < 0.1f ) {
						sr *= 10.0f;
						sx = 1.0f + -0.5f*sr;
						sy = 1.0f + -0.5f*sr;
					}
					else {
						sr = (sr - 0.1f) * (1.0f / (1.0f - 0.1f));
						sx = 0.5f + 0.5f*sr;
						sy = 0.5f + 0.5f*sr;
					}
					s.x = ptcl.scale_x * sx;
					s.y = ptcl.scale_y * sy;

					// 透過
					float alpha;
					float ar = ratio;
					// Alpha rises over the first 20% of life and then falls to 0. Example: ratio
					// 0.6 gives ar 0.5 and alpha 0.5.
					if( ar < 0.2f ) {
						ar *= 5.0f;
						alpha = ar;
					}
					else {
						ar = (ar-0.2f) * (1.0f/(1.0f-0.2f));
						alpha = 1.0f - ar;
					}
					col.a = c.a * alpha;

					// UVアニメーション
					if((ptcl.unique & 0x00010000) == 0) {
						left.x = axis_right.x;
						right.x = axis_left.x;
					}
					else {
						left.x = axis_left.x;
						right.x = axis_right.x;
					}

					if((ptcl.unique & 0x00020000) == 0) {
						left.y = axis_right.y;
						right.y = axis_left.y;
					}
					else {
						left.y = axis_left.y;
						right.y = axis_right.y;
					}

					// 座標
					if(load_trs) {
						// Transform込み
						vtx_pos.x = ptcl.pos.x * scale.x;
						vtx_pos.y = ptcl.pos.y * scale.y;
						vtx_pos.z = ptcl.pos.z * scale.z;
					}
					else {
						// Transform無し
						vtx_pos = ptcl.pos;
					}
					// Translation is added before Rot2VecBB and removed after it, so SetVtxPos
					// receives the rotated, scaled offset without translate.
					mtx_rot.GetRotate( out vtx_pos, ref vtx_pos );

					vtx_pos.x += translate.x;
					vtx_pos.y += translate.y;
					vtx_pos.z += translate.z;
				
					// 座標、トップバッファ、「右ベクトル」「上ベクトル」に変換
					Rot2VecBB(out vec_x, out vec_y, ref rot );	// クォータニオンから「右ベクトル」「上ベクトル」を求める

					vtx_pos.x -= translate.x;
					vtx_pos.y -= translate.y;
					vtx_pos.z -= translate.z;
					
					// Quad size is the particle's scale times the effect's scale; scale comes from
					// GetTRS even when load_trs is false.
					float axx = s.x * scale.x;
					float axy = s.y * scale.y;

					vec_x.x *= axx;
					vec_x.y *= axx;
					vec_x.z *= axx;
					vec_y.x *= axy;
					vec_y.y *= axy;
					vec_y.z *= axy;

					SetVtxPos(vtx,ref vtx_pos, ref vec_x, ref vec_y);
					
					// UV
					SetVtxUV(uvs, vtx, ref left, ref right);

					// 頂点カラー
					if(update_color) {
						SetVtxColor(cols, vtx, ref col);
					} 
					else {
						SetVtxAlpha(cols, vtx, ref col);
					}

					if(--cnt == 0) { break; } // 全使用数更新完了
				} // パーティクルブロック終端
			} // ブロック終端
		}
		#endregion

		#region ヘルパ
		/// <summary>
		/// Per-slot state. frame is float.MaxValue while free, negative for a pending backdate, and
		/// otherwise the frames lived.
		/// </summary>
		class Ptcl
		{
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
			public float frame = float.MaxValue;	// fpsはなんでもよい

			public Ptcl() {}
		}

		/// <summary>
		/// A block is 16 slots sharing a run of vertices that starts at idx_top; use_count lets
		/// MainStep skip empty blocks and stop early.
		/// </summary>
		class Block
		{
			public const int MAX_PTCL = 16;	// 1ブロックに含むパーティクル数

			public int use_count;	// 現在の使用数
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[Block.MAX_PTCL];

			public Block(int idx) 
			{
				idx_top = idx;
				for(int j = 0;j < Block.MAX_PTCL;j++)
				{
					ptcls[j] = new Ptcl();
				}
			}
		}
		#endregion

		#region フィールド
		// 頂点ブロックID管理テーブル
		private Block[] m_blocks = new Block[2];
		#endregion
	} // class EeL_btl_crumble01_km02_a02p2
} // namespace eel
