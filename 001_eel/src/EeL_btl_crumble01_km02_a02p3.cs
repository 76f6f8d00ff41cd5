/*
 * Emits and animates pooled smoke billboards for one part of a particle effect. Init builds four
 * blocks of 16 slots, each slot owning 4 vertices. While the plug is enabled, updateMain emits up
 * to four particles per 2-frame interval, each taking a random start in a flat square and two
 * drift vectors fixed from the plug's rotation and scale at emission. MainStep ages, moves and
 * retires live slots, shrinks them, steps a 4x4 flipbook of UV cells, and adds the drift before
 * writing vertices. Update then pushes vertices and UVs to the mesh. A frame of float.MaxValue
 * marks a free slot, shared by emission, MainStep and Ptcl.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
	// EeL_btl_crumble01_km02_a02 : 石片飛び散る系
	// Parts3:地面から弾ける石（煙）
	internal class EeL_btl_crumble01_km02_a02p3 : rymFXParticle2Base
	{
		#region インスタンス
		// コンストラクタ
		public EeL_btl_crumble01_km02_a02p3() : base(3) {}
		#endregion

		#region 初期化
		// 初期化
		public override void Init()
		{
			// 最大パーティクル数
			m_max_ptcl_num = 60;
			// UVアニメーション用座標計算
			Vector2[] uvs = new Vector2[4]{
				new Vector2(0.00f, 0.00f),
				new Vector2(0.00f, 0.00f),
				new Vector2(0.00f, 0.00f),
				new Vector2(0.00f, 0.00f),
			};
			// パーティクル初期化
			InitMesh(	64, m_plug.real_color * new Color(1.00f, 1.00f, 1.00f, 1.0f), uvs);	// 最大頂点数,色,uv
			// 頂点ブロック初期化
			for(int i = 0;i < 4;i++) {
				// Blocks start at vertices 0, 64, 128 and 192, matching the idx_top + i*4 used in
				// MainStep.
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
				if(m_emit_frame <= 0)
				{
					// 最初から最後まで等間隔でパーティクルが出るように計算
					Vector3 translate = m_plug.transform.position;
					Quaternion rotate = m_plug.transform.rotation;
					rymMatrix3x3 mtx_rot = new rymMatrix3x3();
					mtx_rot.FromQuaternion( ref rotate );
					Vector3 scale = m_plug.transform.lossyScale;
					
					// A scale within 1e-6 of 1 on all axes is flagged by setting scale.x to
					// float.MaxValue, which tells the code below to skip the multiply.
					if(Mathf.Abs(1.0f - scale.x) < 0.000001f &&
						Mathf.Abs(1.0f - scale.y) < 0.000001f &&
						Mathf.Abs(1.0f - scale.z) < 0.000001f) {
						scale.x = float.MaxValue;
					}

					while(m_emit_frame <= 0)
					{
						float start_frame = frame;
						float ptcl_ratio = start_frame / m_plug.frame_num;

						for(int j = 4; j > 0; j--) {
							// パーティクルの寿命
							float ptcl_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);

							// A particle backdated past its whole life would already be dead, so
							// it is skipped.
							if(m_emit_frame < -ptcl_life) {
								continue;
							}

							// パーティクルの設定
							Ptcl ptcl = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							for(int i = 4 * Block.MAX_PTCL; i > 0; )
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
								if(++find_y >= 4) { find_y = 0; }
							}
							// The outer loop resets find_x and advances find_y after a hit, so the
							// cursor ends at slot 0 of the following block, wrapping to 0 after
							// block 3.
							m_find_x = find_x;
							m_find_y = find_y;
							
							if(ptcl == null) { continue; }

							// 発生位置に配置
							ptcl.life = ptcl_life;
							// Negative backdate; MainStep turns it into a positive frame count on
							// the first step.
							ptcl.frame = m_emit_frame;		// 発生した時間分マイナスさせているのは、ずれを考慮

							// 座標
							ptcl.init_pos = translate;
							// fv0 is (0, 0.04, -0.04) passed through mtx_rot and scale and gives
							// drift that grows linearly with frame. fv1 is (0, -0.002, 0) and
							// gives drift that grows quadratically. Both are fixed here, so later
							// transform changes do not affect them.
							mtx_rot.GetRotate( out ptcl.fv0, 0, 0.04f, -0.04f );
							if(scale.x != float.MaxValue) {
								ptcl.fv0.x *= scale.x;
								ptcl.fv0.y *= scale.y;
								ptcl.fv0.z *= scale.z;
							}
							mtx_rot.GetRotate( out ptcl.fv1, 0, -0.002f, 0 );
							if(scale.x != float.MaxValue) {
								ptcl.fv1.x *= scale.x;
								ptcl.fv1.y *= scale.y;
								ptcl.fv1.z *= scale.z;
							}
							// Starts lie in a flat square on the local XY plane, and the direction
							// below points away from its centre.
							ptcl.pos.x = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.y = m_rand.GetFloatSymmetry(0.8f);
							ptcl.pos.z = 0;
							
							// 回転
							float rot_z = m_rand.GetFloatSymmetry(360.0f*rymUtil.DEG2RAD);
							rymUtil.QuaternionZXY( out ptcl.rot, rot_z, 0, 0 );

							// ベクトル
							ptcl.speed = ptcl.pos;
							ptcl.speed.Normalize();
							rymUtil.RotateZXY( ref ptcl.speed, m_rand.GetFloatSymmetry(30.0f*rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30.0f*rymUtil.DEG2RAD), m_rand.GetFloatSymmetry(30.0f*rymUtil.DEG2RAD) );

							// スケール
							float sx, sy;
							// Width and height are drawn separately, so quads are not square.
							sx = 0.2f + m_rand.GetFloatSymmetry(0.125f);
							sy = 0.2f + m_rand.GetFloatSymmetry(0.125f);

							ptcl.scale_x = sx;
							ptcl.scale_y = sy;

							// 演出
							ptcl.unique = m_rand.GetUIntMax();
						}
						m_emit_frame += 2.0f;// 排出間隔
					}
				}
			}

			MainStep( elapsed_frame );	// 計算を進める
		}

		/// <summary>
		/// Corners of a 4x4 atlas, each cell 0.25 wide, listed row by row from the top row (v=0.75)
		/// down. MainStep picks one by index.
		/// </summary>
		private static Vector2[] ms_uvs = new Vector2[]{ new Vector2(0.00f, 0.750f),
														 new Vector2(0.25f, 0.750f),
														 new Vector2(0.50f, 0.750f),
														 new Vector2(0.75f, 0.750f),
														 new Vector2(0.00f, 0.500f),
														 new Vector2(0.25f, 0.500f),
														 new Vector2(0.50f, 0.500f),
														 new Vector2(0.75f, 0.500f),
													 	 new Vector2(0.00f, 0.250f),
														 new Vector2(0.25f, 0.250f),
														 new Vector2(0.50f, 0.250f),
														 new Vector2(0.75f, 0.250f),
														 new Vector2(0.00f, 0.000f),
														 new Vector2(0.25f, 0.000f),
														 new Vector2(0.50f, 0.000f),
														 new Vector2(0.75f, 0.000f) };
		// パーティクル計算を進める
		private void MainStep(float elapsed_frame) 
		{
			Vector3 translate, scale, vtx_pos, vec_x, vec_y;
			Quaternion rotate;
			rymMatrix3x3 mtx_rot;
			bool load_trs = GetTRS(out translate, out rotate, out scale, out mtx_rot, out vtx_pos, out vec_x, out vec_y);

			bool update_time = elapsed_frame > 0;	// 計算を進める

			Vector2 axis_left = new Vector2(0, 0);
			Vector2 axis_right = new Vector2(1, 1);
			Vector2 left = new Vector2();
			Vector2 right = new Vector2();
			// Untinted copy of the plug color. It is written only when update_color is set, and
			// alpha is never changed per particle.
			Color c = new Color( m_plug.real_color.r, m_plug.real_color.g, m_plug.real_color.b, m_plug.real_color.a );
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
						frac = 0.04f * frac;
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
					// Scale falls with ratio squared. Example: ratio 0.5 gives 1 - 0.8*0.25 = 0.8,
					// and the end of life gives 0.2.
					ratio = ratio*ratio;
					sx = 1.0f - 0.8f*ratio;
					sy = 1.0f - 0.8f*ratio;
					
					s.x = ptcl.scale_x * sx;
					s.y = ptcl.scale_y * sy;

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
					
					
					// uv_t is frame/16 wrapped into 0..1, and m = floor(15.999*uv_t) is always
					// 0..15. Example: frame 20 gives 1.25, which wraps to 0.25, so m = 3 (cell
					// u=0.75, v=0.75).
					float uv_t = ptcl.frame * 0.0625f;
					if(uv_t > 1.0f) {
						uv_t %= 1.0f;
					}
					uint m = (uint)(15.999f * uv_t);

					
					// With the bit clear, left is cell.x+0.25 and right is cell.x; with it set,
					// left is cell.x and right is cell.x+0.25. Either way the same cell is used,
					// mirrored or not.
					if((ptcl.unique & 0x00010000) == 0) {
						left.x = left.x - (1.0f-ms_uvs[m].x) + 0.25f;
						right.x = left.x - 0.25f;
					}
					else {
						left.x = left.x + ms_uvs[m].x;
						right.x = left.x + 0.25f;
					}

					if((ptcl.unique & 0x00020000) == 0) {
						left.y = left.y - (1.0f-ms_uvs[m].y) + 0.25f;
						right.y = left.y - 0.25f;
					}
					else {
						left.y = left.y + ms_uvs[m].y;
						right.y = left.y + 0.25f;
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
					mtx_rot.GetRotate( out vtx_pos, ref vtx_pos );

					vtx_pos.x += translate.x;
					vtx_pos.y += translate.y;
					vtx_pos.z += translate.z;
					
					// Drift is added in world space: frame*fv0 plus frame*(frame+1)/2*fv1.
					// Example: at frame 10 on unit scale with no rotation, y gains 0.4 - 0.11 =
					// 0.29.
					ratio = ptcl.frame;
					vtx_pos.x += ratio * ptcl.fv0.x;
					vtx_pos.y += ratio * ptcl.fv0.y;
					vtx_pos.z += ratio * ptcl.fv0.z;

					ratio = ptcl.frame;
					ratio *= (ratio+1.0f)*0.5f;
					vtx_pos.x += ratio * ptcl.fv1.x;
					vtx_pos.y += ratio * ptcl.fv1.y;
					vtx_pos.z += ratio * ptcl.fv1.z;
				
					// 座標、トップバッファ、「右ベクトル」「上ベクトル」に変換
					Rot2VecBB(out vec_x, out vec_y, ref rot );	// クォータニオンから「右ベクトル」「上ベクトル」を求める
					
					// Removing translate here keeps the fv0 and fv1 drift but drops the plug
					// position, so SetVtxPos gets an offset.
					vtx_pos.x -= translate.x;
					vtx_pos.y -= translate.y;
					vtx_pos.z -= translate.z;
					// Quad size is the particle's shrinking scale times the effect scale from
					// GetTRS.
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
						// Color is written only when an update is flagged; otherwise the vertex
						// colors stay as they were.
						SetVtxColor(cols, vtx, ref c);
					}
					
					// Stops once every live slot counted in use_count has been written.
					if(--cnt == 0) { break; } // 全使用数更新完了
				} // パーティクルブロック終端
			} // ブロック終端
		}
		#endregion

		#region ヘルパ
		/// <summary>
		/// Per-slot state. fv0 and fv1 hold this particle's drift vectors, and frame is
		/// float.MaxValue while the slot is free.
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
			public Vector3 fv0;
			public Vector3 fv1;
			public float frame = float.MaxValue;	// fpsはなんでもよい

			public Ptcl() {}
		}

		/// <summary>
		/// A block is 16 slots whose quads take consecutive vertices from idx_top; use_count lets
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
		private Block[] m_blocks = new Block[4];
		#endregion
	} // class EeL_btl_crumble01_km02_a02p3
} // namespace eel
