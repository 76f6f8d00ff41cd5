/*
 * Simulates small falling billboard particles in 32 slots split over two 16-slot blocks. While the
 * plug is enabled and CanEmit allows, UpdateParticle spawns one particle per two elapsed frames
 * into a free slot found from a shared cursor. UpdateParticle2 then ages, moves and drops each
 * live particle and writes its quad's vertices, UVs and color. Update finally hands the vertex and
 * UV arrays back to the mesh.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;
namespace eel
{
	// particle3(通常パーティクル)のクラスを作る.
	//   基底クラスとかの面倒なものは頼んだ (=゜ω゜)
	internal class EeL_btl_crumble02_km02_a06p3 : rymFXParticle2Base
	{
		class Ptcl {
			public Vector3 pos;
			public Vector3 init_pos;
			public float life;
			/// <summary>
			/// float.MaxValue marks a free slot, and a negative value marks a fresh spawn that is
			/// still owed its overdue frames; any other value is the particle's age in frames.
			/// </summary>
			public float frame = float.MaxValue;
			public Vector3 speed;
			public Quaternion rot;
			public float scale_x, scale_y;
			public uint unique;
			/// <summary>
			/// w0 and w1 are the speed factor at birth and at death, and w2 and w3 are the start
			/// and end of the extra spin angle.
			/// </summary>
			public float w0, w1, w2, w3;
		};
		
		class Block {
			public int use_count;
			/// <summary>
			/// Slot i owns four vertices starting at idx_top + 4*i, so block 0 covers vertices
			/// 0..63 and block 1 covers 64..127.
			/// </summary>
			public int idx_top;
			public Ptcl[] ptcls = new Ptcl[16];
			public Block(int idx) {
				idx_top = idx;
				for (int i=0; i<16; i++) {
					ptcls[i] = new Ptcl();
				}
			}
		};
		
		Block[] m_blocks =  new Block[2];
		
		// 親クラスでやってくれていることは言わなくてよい
		public EeL_btl_crumble02_km02_a06p3() : base(3)
		{
		}
		
		// initは必ずオーバーライドして、どのような動きをするかを記載してください。
		// この関数の完了時にFXのプラグインの状態が初期化されます。
		public override void Init()
		{	
			
		//-- パーティクル初期化
			// ptcl_num
			m_max_ptcl_num = 30;
			
			var empty = new Vector2[4 * 1];
			InitMesh(4*8, new Color(0.502935f, 0.502935f, 0.502935f, 1.0f) * m_plug.real_color, empty);
			
			for (int i=0; i<2; i++) {
				m_blocks[i] = new Block(64 * i);
			}
		}
		
		// Updateは必ずする! 基本的に動きはすべてここにかく〜。
		public override void Update(Camera camera, float elapsed_frame)
		{
			UpdateParticle(elapsed_frame,  m_fx.GetCurFrame(), true);
			
			// 参照上書き
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;		
		}
		
		void UpdateParticle(float elapsed_frame, float cur_frame, bool enable_skip)
		{
			float frame = cur_frame - m_plug.start;
			bool is_enable = m_plug.IsEnable( cur_frame );
			
			//-- 放出
			if (is_enable && CanEmit()) {
				// Each pass of the loop below adds 2 to the countdown. Example: m_emit_frame 1 and
				// elapsed 5 give -4, so passes at -4, -2 and 0 spawn three particles that are 4, 2
				// and 0 frames overdue.
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					var emit_pos0 = m_plug.transform.position;
					for (;m_emit_frame <= 0; m_emit_frame += 2)
					{
						float cur_frame2 = frame;	// カレントフレーム
						float emit_frame_label = cur_frame2 / m_plug.frame_num; 	// 放出ラベル
						
						// A particle overdue by more than its lifetime would already be dead, so
						// it takes no slot and the loop moves on.
						float emit_frame = -m_emit_frame;
						float max_life = 90.0f + m_rand.GetFloatSymmetry(30.0f);
						//-- 放出してない.
						if (emit_frame > max_life)
							continue;
						
						Ptcl put = null;
						int find_x = m_find_x;
						int find_y = m_find_y;
						// Scans up to 32 slots from the cursor, wrapping from the last block back
						// to block 0; a hit claims the slot and raises both live counters.
						for (int i=8*4; i>0; ) {
							var block = m_blocks[find_y];
							for (; find_x < 16; ++find_x, --i) {
								if (block.ptcls[find_x].frame== float.MaxValue) {
									put = block.ptcls[find_x];
									block.use_count ++;
									m_active_num ++;
									m_find_x = find_x + 1;
									m_find_y = find_y;
									i = 0;
									break;
								}
							}
							find_x = 0;
							
							if (++find_y >= 2)
								find_y = 0;
						}
						// The cursor ends at slot 0 of the block after the last one visited, which
						// replaces the position written on a hit.
						m_find_x = find_x;
						m_find_y = find_y;
						
						if (put == null)
							continue;

						// 設定・初期化
						put.life = max_life;						
						// Stored negative so that the first UpdateParticle2 pass ages the particle
						// by its overdue frames instead of by elapsed_frame.
						put.frame = -emit_frame;
						put.init_pos = emit_pos0;
										
						put.pos.x = m_rand.GetFloatSymmetry(4.0f);
						put.pos.y = m_rand.GetFloatSymmetry(0.5f);
						put.pos.z = 0;					
												
						float angle = m_rand.GetFloatSymmetry(6.283185f);
						rymUtil.QuaternionZXY(out put.rot, angle,0,0);
						
						put.speed.x = 0.0f;
						put.speed.y = -0.173648f;
						put.speed.z = -0.984808f;
						rymUtil.RotateZXY(ref put.speed, m_rand.GetFloatSymmetry(0.174533f), m_rand.GetFloatSymmetry(0.174533f), m_rand.GetFloatSymmetry(0.174533f));
			
						float scale_x, scale_y;
						scale_x = 0.25f + m_rand.GetFloatSymmetry(0.1f);
						scale_y = 0.25f + m_rand.GetFloatSymmetry(0.1f);
						put.scale_x = scale_x;
						put.scale_y = scale_y;
						// Bits 16 and 17 of this value later decide whether the quad's U and V are
						// mirrored.
						put.unique = m_rand.GetUIntMax();
						
						put.w0 = 0.12f + m_rand.GetFloatSymmetry(0.03f);
						put.w1 = 0.04f + m_rand.GetFloatSymmetry(0.01f);
						put.w2 = 0;
						put.w3 = m_rand.GetFloatSymmetry(3.141593f);
						
						
					}
				}
			}
			
			UpdateParticle2( elapsed_frame );
		}
		
		
		void UpdateParticle2(float elapsed_frame)
		{		
			// === 表示更新 ===
			Vector3 center_pos;
			Quaternion plug_rot;
			Vector3 plug_scl;
			rymMatrix3x3 mtxRotXYZ;
			Vector3 pvCameraPos;
			Vector3 right, up;
			bool is_enable_scl = GetTRS(out center_pos, /* out */ out plug_rot, out plug_scl, /* out */ out mtxRotXYZ,  /* out */ out pvCameraPos,  /* out */ out right, /* out */ out up);		
			// When elapsed_frame is zero, nothing ages, moves or dies, and the quads are only
			// rebuilt from stored state.
			bool update_p = elapsed_frame > 0;
			
			//-- UV
			Vector2 minUV = new Vector2(0, 0);
			Vector2 maxUV = new Vector2(1, 1);
			Vector2 left_top = new Vector2(), right_bottom = new Vector2();
			
			// Vertex Color
			Color pointColor = new Color(
				m_plug.real_color.r * 0.502935f,
				m_plug.real_color.g * 0.502935f,
				m_plug.real_color.b * 0.502935f,
				m_plug.real_color.a
				);
			bool update_color = m_plug.update_color || m_update_color;
			
			Quaternion rot = new Quaternion();
			Vector3 scl = new Vector3(1,1,1);
			
			var mesh_uvs = m_uvs;
			var mesh_colors = m_colors;

			foreach (var block in m_blocks)
			{
				if (block == null)
					break;
				
				if (block.use_count <= 0)
					continue;

				int use_count = block.use_count;
				
				for (int i = 15; i >= 0; --i) {
					var put = block.ptcls[i];
					if (put.frame== float.MaxValue)
						continue;
					
					int idx = block.idx_top + (i << 2);
					//frameから時間求めます
					float frame, life, delta;
					if (update_p) {
						// フレームを進めます
						// マイナスだった場合は、符号反転して結果を格納する。
						if (put.frame >= 0) {
							delta = elapsed_frame;
							put.frame = put.frame + delta;
							
						} else {
							
							// Example: a fresh spawn stored as -4 becomes age 4 and moves by a
							// delta of 4 on this pass.
							delta = -put.frame;
							put.frame = delta;
						}
				
						if (put.frame > put.life) {
							// 死亡
							ClearVtx(idx);
							put.frame = float.MaxValue;
							block.use_count --;
							m_active_num --;
							if (-- use_count == 0)
								break;
							continue;
						}
	
						// つづき
						frame = put.frame;

						// 座標・ローカルフレームまでの時間
						life = frame / put.life;
	

							// Example: w0 0.12, w1 0.04 and life 0.5 give 0.12 - 0.08 * 0.25 =
							// 0.10, so the particle moves 0.10 * delta along its speed vector.
							float speed = put.w0 + (put.w1 - put.w0) * (life* life);
							
							delta = speed * delta;

						
						
						
						put.pos.x = put.pos.x + put.speed.x * delta;
						put.pos.y = put.pos.y + put.speed.y * delta;
						put.pos.z = put.pos.z + put.speed.z * delta;
						
					} else {
						frame = put.frame;
					
						life = frame / put.life;
						


					}
					
					// 回転
					float angle2 = put.w2 + (put.w3 - put.w2) * life;
					// The spin runs linearly from w2 to w3 over the particle's life and is
					// multiplied onto the spawn rotation.
					rymUtil.QuaternionZXY(out rot, angle2, 0, 0);
					rymUtil.QuaternionMul(ref rot, ref put.rot);
					
					// スケール
			        float scale_x,scale_y;
			        {
				        // The factor 1 - 0.6 * life^2 gives 1.0 at birth, 0.85 at half life and
				        // 0.4 at death.
				        float time = life;
						time *= time;
						scale_x = 1.0f - 0.6f * time;
						scale_y = 1.0f - 0.6f * time;
					}
					scl.x = put.scale_x * scale_x;
					scl.y = put.scale_y * scale_y;

					
					
					// UV
					
					if ((put.unique & 65536) == 0) { // U入れ替え
						// When bit 16 is clear, U runs from 1 to 0 across the quad, mirroring it;
						// bit 17 does the same for V.
						left_top.x = maxUV.x;
						right_bottom.x = minUV.x;
					} else {
						left_top.x = minUV.x;
						right_bottom.x = maxUV.x;
					}
					if ((put.unique & 131072) == 0) { // V入れ替え
						left_top.y = maxUV.y;
						right_bottom.y = minUV.y;
					} else {
						left_top.y = minUV.y;
						right_bottom.y = maxUV.y;
					}
					
										
					// === 回転 + スケール ===
					Vector3 pos;
					if (is_enable_scl) {
							pos.x = put.pos.x * plug_scl.x;
							pos.y = put.pos.y * plug_scl.y;
							pos.z = put.pos.z * plug_scl.z;			

					} else {
						pos = put.pos;
					}
	
					mtxRotXYZ.GetRotate(out pos /*out*/, ref pos);


					pos.x = pos.x + center_pos.x;
					pos.y = pos.y + center_pos.y;
					pos.z = pos.z + center_pos.z;	
	
					//重力ゾーン
					
					float g_frame = put.frame;

						float temporary_put_frame = g_frame;
						// The drop is 0.002 times the triangular number of the age, recomputed on
						// each pass rather than stored. Example: frame 10 gives 55, which is a
						// fall of 0.11.
						float gravity = temporary_put_frame * 0.5f * (temporary_put_frame + 1);
						float gravity_height = -0.002f * gravity;
						
						pos.y = pos.y + gravity_height;
					
					// Adding and then subtracting center_pos cancels out, so SetVtxPos receives
					// the rotated offset plus the drop.
					Rot2VecBB(out right /*out*/, out up /*out*/, ref rot);
					pos.x = pos.x - center_pos.x;
					pos.y = pos.y - center_pos.y;
					pos.z = pos.z - center_pos.z;
					
					//各種スケール値も込みでVECTORに伸縮させよう。
					float scalex = scl.x * plug_scl.x;
					float scaley = scl.y * plug_scl.y;
					right.x = right.x * scalex;right.y = right.y * scalex;right.z = right.z * scalex;
					up.x = up.x * scaley;up.y = up.y * scaley;up.z = up.z * scaley;	
					
					//utilに投げる

					SetVtxPos(idx, ref pos, ref right, ref up);
					SetVtxUV(mesh_uvs, idx, ref left_top, ref right_bottom);
					
					if (update_color) {
						SetVtxColor(mesh_colors, idx, ref pointColor);
					}

					// Stops once every live slot in this block has been visited.
					if (-- use_count == 0)
						break;
				}
			}

		}
		
	};
}
