/*
 * Simulates fading billboard particles that start inside a narrow, tall volume and drift outward
 * while slowing to rest. While the plug is enabled and CanEmit allows, UpdateParticle spawns two
 * particles per two elapsed frames into free slots of two 16-slot blocks, found from a shared
 * cursor. UpdateParticle2 ages each live particle, eases its speed, scales and fades it, and
 * writes its quad's vertices, UVs and color. Update then hands the vertex and UV arrays back to
 * the mesh.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;
namespace eel
{
	// particle3(通常パーティクル)のクラスを作る.
	//   基底クラスとかの面倒なものは頼んだ (=゜ω゜)
	internal class EeL_btl_crumble02_km03_a02p0 : rymFXParticle2Base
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
		};
		
		class Block {
			public int use_count;
			/// <summary>
			/// Slot i uses four vertices starting at idx_top + 4*i, so block 0 covers 0..63 and
			/// block 1 covers 64..127.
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
		public EeL_btl_crumble02_km03_a02p0() : base(0)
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
			InitMesh(4*8, new Color(0.502935f, 0.502935f, 0.491194f, 1.0f) * m_plug.real_color, empty);
			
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
				m_emit_frame -= elapsed_frame;
				if (m_emit_frame <= 0) {
					var emit_pos0 = m_plug.transform.position;
					// Each pass spawns up to two particles and adds 2 frames. Example:
					// m_emit_frame 0.5 and elapsed 3 give -2.5, so passes at -2.5 and -0.5 spawn
					// four particles and the countdown ends at 1.5.
					while (m_emit_frame <= 0)
					{
						float cur_frame2 = frame;	// カレントフレーム
						float emit_frame_label = cur_frame2 / m_plug.frame_num; 	// 放出ラベル
						
						int i = 2;
						float emit_frame = -m_emit_frame;
						for (; i>0; --i) {
							// Each particle of the pair draws its own lifetime, so one may be
							// skipped as already dead while the other still spawns.
							float max_life = 45.0f + m_rand.GetFloatSymmetry(15.0f);
							//-- 放出してない.
							if (emit_frame > max_life)
								continue;

							Ptcl put = null;
							int find_x = m_find_x;
							int find_y = m_find_y;
							// Scans up to 32 slots from the cursor, wrapping back to block 0; a
							// hit claims the slot and raises both live counters.
							for (int j=32; j>0; ) {
								var block = m_blocks[find_y];
								for (; find_x < 16; ++find_x, --j) {
									if (block.ptcls[find_x].frame== float.MaxValue) {
										put = block.ptcls[find_x];
										block.use_count ++;
										m_active_num ++;
										m_find_x = find_x + 1;
										m_find_y = find_y;
										j = 0;
										break;
									}
								}
								find_x = 0;
								
								if (++find_y >= 2)
									find_y = 0;
							}
							// The cursor ends at slot 0 of the block after the last one visited,
							// which replaces the position set on a hit.
							m_find_x = find_x;
							m_find_y = find_y;
							
							if (put == null)
								continue;
										
							// 設定・初期化
							put.life = max_life;
							// Stored negative so that the first UpdateParticle2 pass ages the
							// particle by its overdue frames rather than by elapsed_frame.
							put.frame = -emit_frame;
							put.init_pos = emit_pos0;

	
							// 球体の内部にポイントを生成
							float sin, cos;			rymSinCos.Get(m_rand.GetFloat(3.141593f), out sin, out cos);
							float sin_cos = m_rand.GetFloat();		// 乱数
							
							// Taking the square root pushes the radius toward 1. x and y then take
							// 0.1 and 0.75 of it, so the spread is narrow in x and tall in y.
							float z_radius_sqrt = rymUtil.FastSqrt(sin_cos);
							put.pos.x = 0.1f * z_radius_sqrt * sin;
							put.pos.y = 0.75f * z_radius_sqrt * cos;
							z_radius_sqrt *= 1.570796f;
							float zz, z_sin;		rymSinCos.Get(z_radius_sqrt, out zz, out z_sin);
							// z is the square root of the second value from rymSinCos.Get, scaled
							// by 1 - s^2 with the sign of s, so it falls on either side. Example:
							// s = -0.5 gives a factor of -0.75.
							float radius_sqrt = m_rand.GetFloatSymmetry();
							if( radius_sqrt >= 0 ){
								radius_sqrt = 1 - radius_sqrt * radius_sqrt;
							}else{
								radius_sqrt = -1 + radius_sqrt * radius_sqrt;
							}
							
							put.pos.z = radius_sqrt*rymUtil.FastSqrt(z_sin);
							
							float angle = 1.570796f + m_rand.GetFloatSymmetry(4.712389f);
							rymUtil.QuaternionZXY(out put.rot, angle,0,0);
							
							// The direction is the spawn offset, normalized and then randomly
							// tilted, so particles fly outward from the center.
							put.speed = put.pos;
							put.speed.Normalize();
							rymUtil.RotateZXY(ref put.speed, m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f), m_rand.GetFloatSymmetry(0.523599f));
	
							//拡大用
							float scale_x, scale_y;
							float a = m_rand.GetFloatSymmetry(0.25f);
							scale_x = 1.0f + a;
							scale_y = 1.0f + a;
							put.scale_x = scale_x;
							put.scale_y = scale_y;
							put.unique = m_rand.GetUIntMax();
						}
						
						
						m_emit_frame += 2.0f;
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
			bool update_p = elapsed_frame > 0;
			
			//-- UV
			Vector2 minUV = new Vector2(0, 0);
			Vector2 maxUV = new Vector2(1, 1);
			Vector2 left_top = new Vector2(), right_bottom = new Vector2();
			
			// Vertex Color 
			Color pointColor;
			pointColor = new Color();
			// Setting this flag makes update_color true below, so each live particle's color,
			// alpha included, goes through SetVtxColor.
			m_update_color = true;			
			pointColor.r= m_plug.real_color.r * 0.502935f;
			pointColor.g= m_plug.real_color.g * 0.502935f;
			pointColor.b= m_plug.real_color.b * 0.491194f;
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
	
						frame = put.frame;
						
						// 座標・ローカルフレームまでの時間
						life = frame / put.life;
																
						{
							// The ease-out 2*life - life^2 scales the speed from 0.04 at birth
							// down to 0 at death. Example: life 0.5 gives 0.75, so the speed is
							// 0.04 * 0.25 = 0.01.
							float speed = -life * (life - 2.0f);
							speed = 0.04f + (0.0f - 0.04f) * speed;
							
							delta = speed * delta;
							
						}

						put.pos.x = put.pos.x + put.speed.x * delta;
						put.pos.y = put.pos.y + put.speed.y * delta;
						put.pos.z = put.pos.z + put.speed.z * delta;
						
					} else {
						frame = put.frame;
					
						life = frame / put.life;
						
				
					}
					
					// 回転
					rot = put.rot;
					
					// スケール
			        float scale_x,scale_y;
			        {
				        // The particle shrinks from 1 to 0.5 over the first tenth of its life,
				        // then grows back to 1 by death, with 1.111111 stretching the remaining
				        // 0.9 onto 0..1. Example: life 0.55 gives 0.75.
				        float time = life;
		
						if (time < 0.1f) {
							time *= 10.0f;
							scale_x = 1.0f + (0.5f - 1.0f) * time;
							scale_y = 1.0f + (0.5f - 1.0f) * time;
										
						} else {
							time = (time - 0.1f) * 1.111111f;
							scale_x = 0.5f + (1.0f - 0.5f) * time;
							scale_y = 0.5f + (1.0f - 0.5f) * time;
						}
					}
					scl.x = put.scale_x * scale_x;
					scl.y = put.scale_y * scale_y;

					
					// マスク アルファー
					float alpha_local;
					{
						// The particle fades in over the first fifth of its life and fades out
						// over the rest. Example: life 0.6 gives (0.6 - 0.2) * 1.25 = 0.5, so
						// alpha is 0.5.
						float time = life;
						
						// w値[0,1]に変換
						if (time < 0.2f) {
							// 0 - 0.2 := 1
							time *= 5.0f;
							alpha_local = time;
						} else {
							// 0.2 - 1.0 := 1.0 - 0.0
							time = (time - 0.2f) * 1.25f;
							alpha_local = 1.0f - time;
						}
					}
					pointColor.a = m_plug.real_color.a * alpha_local;

					
					
					// UV
					if ((put.unique & 65536) == 0) { // U入れ替え
						// When bit 16 is clear, U is mirrored across the quad; bit 17 does the
						// same for V below.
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
	
					// The particle's fixed spawn rotation gives the billboard axes. center_pos is
					// added and then removed again, so SetVtxPos receives the rotated offset.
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
					
 					//-- UV

					SetVtxUV(mesh_uvs, idx, ref left_top, ref right_bottom);					
					if (update_color) {
						SetVtxColor(mesh_colors, idx, ref pointColor);
					} else {
						SetVtxAlpha(mesh_colors, idx, ref pointColor);
					}

					if (-- use_count == 0)
						break;
				}
			}

		}
		
	};
}
